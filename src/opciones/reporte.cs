/*
 * Writes a letter-size PDF report from the rows of a DataGridView with iTextSharp and then opens
 * it. reporteGeneral adds three tables in order. First comes a centred issuer block built from the
 * emisor array. Next is a grid table whose first row comes from headers and whose body copies
 * every grid column except those named Estatus. Last is a small totals table. While copying rows
 * it sums the column at grid index 4 into importe, which feeds the total cell and the
 * amount-in-words text. The file is created or overwritten at the full path of nombreReporte,
 * closed, and then handed to Process.Start.
 */
using System;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace Punto_de_Venta.opciones
{
    /// <summary>
    /// Has no fields; each call to reporteGeneral builds, writes and closes its own document.
    /// </summary>
    class reporte
    {
        /// <summary>
        /// Preconditions: emisor needs at least nine entries, because indexes 0 to 8 are read.
        /// medidaCeldas needs one relative width per entry in headers. headers should count the
        /// grid columns that are copied, meaning every column not named Estatus. Cells are added
        /// left to right, and the table starts a new row after every headers.Length cells, so a
        /// different count moves values under the wrong headers.
        /// </summary>
        public void reporteGeneral(DataGridView dgv, string[] emisor, string nombreReporte, string[] headers, float[] medidaCeldas)
        {
            //inicializar documento
            Document document = new Document(PageSize.Letter, 20, 20, 50, 50);
                //para poner el nombre y url del pdf
            String dondeGuardar = Path.GetFullPath(nombreReporte);  
            // GetInstance ties the writer to the document and must come before Open.
            // FileMode.Create replaces any existing file with the same name. A relative
            // nombreReporte was resolved against the process working directory by GetFullPath just
            // above.
            PdfWriter.GetInstance(document, new FileStream(dondeGuardar, FileMode.Create));
            // Open must precede every Add; the tables below appear in the PDF in the order they
            // are added.
            document.Open();

            //Fuentes que se utilizaran
            Font FuenteConcepto = FontFactory.GetFont("Helvetica", 10, Font.BOLD, BaseColor.Black);
            // Bold 7-point font for the header row, the money cells and the totals table.
            Font FuenteReq = FontFactory.GetFont("Helvetica", 7, Font.BOLD);
            // Regular 7-point font for every copied grid cell except the one at grid index 4.
            Font FuenteTableInfo = FontFactory.GetFont("Helvetica", 7, Font.NORMAL);
            Font FuenteCredenciales = FontFactory.GetFont("Helvetica", 7, Font.NORMAL, BaseColor.Gray);

            //Celdas Emisor//
            PdfPTable tableEmisorInfo = new PdfPTable(1);
            //Indicamos el ancho de las columnas
            float[] medidaCeldasEMISOR = new float[] { 10f};
            // With a single column, the relative width of 10 has no visible effect; the one cell
            // takes the whole table width.
            tableEmisorInfo.SetWidths(medidaCeldasEMISOR);
            PdfPCell cell;

            // First three lines of the issuer text: emisor[1]; RFC: followed by emisor[0]; then
            // emisor[2] and emisor[4] separated by a space, a comma and emisor[6].
            String strInfoEmisor = emisor[1] + "\nRFC:" + emisor[0] + "\n" + emisor[2] + " " + emisor[4] + ", " + emisor[6];
            // Fourth line: emisor[7], emisor[8], then CP: and emisor[5]. With emisor[7]=X,
            // emisor[8]=Y and emisor[5]=12345 it reads X, Y. CP: 12345.
            strInfoEmisor +="\n"+emisor[7] + ", " + emisor[8]+". CP: "+emisor[5];

            // The newline characters inside the phrase make the one cell show four lines in the
            // bold 10-point font.
            cell = new PdfPCell(new Phrase(strInfoEmisor, FuenteConcepto));
            cell.HorizontalAlignment = Element.ALIGN_CENTER;

            // A white border on the white page leaves the issuer block with no visible frame.
            cell.BorderColor = BaseColor.White;
            tableEmisorInfo.AddCell(cell);

            // 10 points above and below separate the issuer block from the page top and from the
            // grid table.
            tableEmisorInfo.SpacingAfter = 10f;
            tableEmisorInfo.SpacingBefore = 10f;

            document.Add(tableEmisorInfo);
            //comienza tabla de headers
            PdfPTable tableConceptos = new PdfPTable(headers.Length);
            // Widths are relative: for three headers with { 1f, 2f, 1f }, the middle column gets
            // half the table width.
            tableConceptos.SetWidths(medidaCeldas);
            // Header cells are added before any data, so they fill the first row of the table.
            foreach (string header in headers)
            {
                PdfPCell c = new PdfPCell(new Phrase(header, FuenteReq));
                c.HorizontalAlignment = Element.ALIGN_CENTER;
                c.VerticalAlignment = Element.ALIGN_TOP;
                c.Colspan = 1;
                // 1 is the numeric value of Element.ALIGN_CENTER, so the cell stays centred.
                c.HorizontalAlignment = 1; //0=Left, 1=Centre, 2=Right
                c.BorderColor = BaseColor.Black;
                // 15 is the sum of the iTextSharp side flags top 1, bottom 2, left 4 and right 8,
                // so all four sides are drawn.
                c.Border = 15; //para indicar que lados tendra
                // Header borders are 0.5 points, thicker than the 0.3 points used for the data
                // cells.
                c.BorderWidthBottom = 0.5f;
                c.BorderWidthLeft = 0.5f;
                c.BorderWidthRight = 0.5f;
                c.BorderWidthTop = 0.5f;
                // More padding than the data rows (10 and 4 points against 5 and 2), so the header
                // row is taller.
                c.PaddingBottom = 10f;
                c.PaddingTop = 4f;
                tableConceptos.AddCell(c);
            }


            //Contenido de la tabla CONCEPTOS
            double iva = 0;
            // Running sum of the column at grid index 4; it becomes the Total cell and the input
            // of the amount-in-words text.
            double importe = 0;
            double total = 0;
            // Read once; the inner loop walks every grid column by index, including the ones it
            // then skips.
            int numCol = dgv.Columns.Count;
            //recorrer todas las filas del dataGridView
            for (int x = 0; x < dgv.Rows.Count; x++)            
            {
                // recorrer todas las columnas de un renglon   
                for (int y = 0; y < numCol; y++)                               
                {
                    // Columns named Estatus are skipped by name, so they produce no cell. The y ==
                    // 4 test below still uses the grid index, which counts Estatus columns too.
                    if (dgv.Columns[y].Name != "Estatus")
                    {
                        PdfPCell a;

                        // Only the column at grid index 4 is treated as money: it is parsed,
                        // formatted, right-aligned and added to importe.
                        if (y == 4) //la celda valor unitario
                        {
                            double value = Convert.ToDouble(dgv[y, x].Value.ToString());
                            // Adds a dollar sign, group separators and two decimals: 1234.5
                            // becomes $ 1,234.50 under a culture that groups with commas and uses
                            // a decimal point.
                            a = new PdfPCell(new Phrase(value.ToString("$ #,##0.00"), FuenteReq));
                            a.HorizontalAlignment = 2; //0=Left, 1=Centre, 2=Right
                            // For two rows holding 10.5 and 4.5 in this column, importe ends at
                            // 15.
                            if (y == 4) importe += value;
                        }
                        else
                        {
                            // Every other cell is copied as its text, unchanged and left-aligned
                            // in the regular font.
                            a = new PdfPCell(new Phrase(dgv[y, x].Value.ToString(), FuenteTableInfo));
                            a.HorizontalAlignment = 0;
                        }
                        a.VerticalAlignment = Element.ALIGN_TOP;
                        a.Colspan = 1;
                        a.BorderColor = BaseColor.Black;
                        // Same all-sides border value as the header cells, drawn thinner at 0.3
                        // points.
                        a.Border = 15; //para indicar que lados tendra
                        a.BorderWidthBottom = 0.3f;
                        a.BorderWidthLeft = 0.3f;
                        a.BorderWidthRight = 0.3f;
                        a.BorderWidthTop = 0.3f;
                        // Less padding than the header row, so data rows are more compact.
                        a.PaddingBottom = 5f;
                        a.PaddingTop = 2f;
                        tableConceptos.AddCell(a);
                    }
                }
            }

            // Keeps the grid table 10 points away from the issuer block above and the totals table
            // below.
            tableConceptos.SpacingBefore = 10f;
            tableConceptos.SpacingAfter = 10f;
            document.Add(tableConceptos);

            //Total
            //La tabla...
            PdfPTable montosContenedor = new PdfPTable(4);
            // The relative widths sum to 3.9, so the first column gets about 58% of the width and
            // each of the other three about 14%.
            float[] medidaCeldatotales = new float[] { 2.25f, 0.55f, .55f, .55f };
            montosContenedor.SetWidths(medidaCeldatotales);

            cantidadLetra cl = new cantidadLetra();
            // The total goes to IngresarCantidad as text with exactly two decimals, so 15 is
            // passed as 15.00, and the result follows the Cantidad Con Letra label.
            String strCantidadLetra = "Cantidad Con Letra: "+cl.IngresarCantidad(importe.ToString("0.00"));

            // Blank filler cell. It spans the first two columns (2.8 of 3.9, about 72% of the
            // width) and up to eight rows, so the Total label and the amount sit in the two
            // right-hand columns.
            cell = new PdfPCell(new Phrase("", FuenteReq));
            cell.HorizontalAlignment = 0; //0=Left, 1=Centre, 2=Right
            cell.VerticalAlignment = Element.ALIGN_TOP;
            // A white border hides the filler's outline, so only the label and amount cells show a
            // frame.
            cell.BorderColor = BaseColor.White;
            cell.Colspan = 2;
            cell.Rowspan = 8;
            cell.BorderWidthBottom = 0.3f;
            cell.BorderWidthLeft = 0.3f;
            cell.BorderWidthRight = 0.3f;
            cell.BorderWidthTop = 0.3f;
            cell.PaddingBottom = 5f;
            cell.PaddingTop = 2f;
            montosContenedor.AddCell(cell);

            //total
            cell = new PdfPCell(new Phrase("Total", FuenteReq));
            // Label cell in the third column, centred.
            cell.HorizontalAlignment = 1; //0=Left, 1=Centre, 2=Right
            cell.VerticalAlignment = Element.ALIGN_TOP;
            cell.BorderColor = BaseColor.Black;
            cell.Border = 15;
            cell.BorderWidthBottom = 0.3f;
            cell.BorderWidthLeft = 0.3f;
            cell.BorderWidthRight = 0.3f;
            cell.BorderWidthTop = 0.3f;
            cell.PaddingBottom = 5f;
            cell.PaddingTop = 2f;
            montosContenedor.AddCell(cell);
            // Amount cell in the fourth column: an importe of 1234567.8 is shown as $
            // 1,234,567.80.
            cell = new PdfPCell(new Phrase("$ " + importe.ToString("#,###,##0.00"), FuenteReq));
            // 2 is the numeric value for right alignment, so amounts line up on their last digit.
            cell.HorizontalAlignment = 2; 
            cell.VerticalAlignment = Element.ALIGN_TOP;
            cell.BorderColor = BaseColor.Black;
            cell.Border = 15;
            cell.BorderWidthBottom = 0.3f;
            cell.BorderWidthLeft = 0.3f;
            cell.BorderWidthRight = 0.3f;
            cell.BorderWidthTop = 0.3f;
            cell.PaddingBottom = 5f;
            cell.PaddingTop = 2f;
            montosContenedor.AddCell(cell);

            // 10 points of space keep the totals table apart from the grid table above.
            montosContenedor.SpacingBefore = 10f;
            montosContenedor.SpacingAfter = 10f;
            document.Add(montosContenedor);

            // Close writes the end of the PDF; the file is complete only after this call, which is
            // why it comes before Process.Start.
            document.Close();
            // Process.Start receives the full path of the new PDF, so the finished report is
            // handed to the system to open.
            Process.Start(dondeGuardar);
            
        }
    }
}
