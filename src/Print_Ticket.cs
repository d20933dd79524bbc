/*
 * Prints receipts on a roll printer through System.Drawing.Printing: callers fill the five public
 * line lists, then call imprimir_ticket, which sizes a page from the line counts and lets a
 * PrintPage handler draw each list from top to bottom in 10-unit steps. imprimir_corte prints a
 * short cash-in-drawer slip from the corte string, and no_imprimir sends a one-unit-tall blank
 * page. Each public print method builds its own PrintDocument with zero margins and a custom paper
 * 203 units wide, then calls Print on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Drawing.Printing;

namespace Punto_de_Venta
{
    public class Print_Ticket 
    {
        /// <summary>
        /// Forces text to exactly 14 characters so the quantity, description and amount columns
        /// line up in the fixed-width font: longer text loses characters from the end, shorter text
        /// gets trailing spaces. For example, "*Leche" (6 characters) gains 8 spaces, while a
        /// 20-character name keeps its first 14.
        /// </summary>
        private string arreglar_cadena_14(string cadena) 
        {
            string text = "";
            var newstring = cadena.ToCharArray().ToList();
            newstring.ToList();

            if (newstring.Count > 14)
            {
                while (newstring.Count() > 14)
                {
                    newstring.RemoveAt((newstring.Count - 1));
                }
            }
            else if(newstring.Count < 14)
            {
                while (newstring.Count < 14)
                {
                    newstring.Add(' ');
                }
            }
            
            
            text = new string(newstring.ToArray());

            return text;
        }
        private void print_document_imprimir_ticket(object sender, PrintPageEventArgs e)
        {
            System.Drawing.Font f_bold = new System.Drawing.Font("Lucida Console", 8, System.Drawing.FontStyle.Bold);
            System.Drawing.Font font = new System.Drawing.Font("Lucida Console", 8, System.Drawing.FontStyle.Regular);

            System.Drawing.SolidBrush s = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            System.Drawing.Graphics g = e.Graphics;


            // y is the running baseline, and each DrawString adds 10 to it before drawing, so the
            // first line lands at 15 and a ticket of N lines ends at 5 + 10·N, the same formula
            // imprimir_ticket uses to size the page.
            int y = 5;

            // header_ticket
            foreach (ticket_header var_ticket_header in this.header_ticket)
            {

                g.DrawString(var_ticket_header.txt_1, font, s, 10, y += 10);

            }

            // subheader_ticket
            foreach (ticket_subheader var_ticket_subheader in this.subheader_ticket)
            {
                g.DrawString(var_ticket_subheader.txt_1, font, s, 10, y += 10);


            }

            // fecha
            g.DrawString("===============================", font, s, 10, y += 10);
            g.DrawString(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString(), f_bold, s, 10, y += 10);

            //productos_ticket
            g.DrawString("-------------------------------", font, s, 10, y += 10);
            // An empty string leaves a blank 10-unit gap between the dashed separator and the
            // column header.
            g.DrawString("", font, s, 10, y += 10);

            // cabecera productos cantidad
            g.DrawString("CANT  DESCRIPCION IMPORTE", font, s, 10, y += 10);

            foreach (ticket_items var_items_ticket in items_ticket)
            {
                // Box sales get an asterisk before the name, and the asterisk counts toward the 14
                // characters, so one fewer name character survives truncation.
                if (var_items_ticket.VentaCaja == true)
                {
                    g.DrawString(var_items_ticket.Cantidad + " " + arreglar_cadena_14("*"+var_items_ticket.Nombre) + " " + "$" + var_items_ticket.Total, font, s, 10, y += 10);
                }
                else
                {
                    g.DrawString(var_items_ticket.Cantidad + " " + arreglar_cadena_14(var_items_ticket.Nombre) + " " + "$" + var_items_ticket.Total, font, s, 10, y += 10);
                }
                
            }

            // total_en_ticket_var
            g.DrawString("===============================", font, s, 10, y += 10);

            foreach (ticket_total var_total_ticket in total_ticket)
            {
                // Label and amount are joined with no separator, so any spacing between them must
                // already be in texto.
                g.DrawString(var_total_ticket.texto + var_total_ticket.cantidad, font, s, 10, y += 10);


            }


            // footer_ticket
            foreach (ticket_footer var_footer_ticket in footer_ticket)
            {
                g.DrawString(var_footer_ticket.text, font, s, 10, y += 10);

            }

            // Stores the final baseline, which equals the height computed before printing because
            // both count the same lines.
            alto_ticket = y;


        }
        public int alto_ticket = 0;
        public List<ticket_header> header_ticket { get; set; }
        public List<ticket_subheader> subheader_ticket { get; set; }
        public List<ticket_items> items_ticket { get; set; }
        public List<ticket_total> total_ticket { get; set; }
        public List<ticket_footer> footer_ticket { get; set; }
        public void imprimir_ticket()
        {
            PrintDocument pd = new PrintDocument();

            // Page height in hundredths of an inch is 5 plus 10 per printed line, and the 6 covers
            // the fixed lines: top separator, date, dashed line, blank line, column header and
            // closing separator. With 2 header, 1 subheader, 3 item, 2 total and 1 footer lines
            // this is 5 + 10·15 = 155. Each list must be non-null here, or Count throws before
            // anything prints.
            alto_ticket = 5 + 10 * (header_ticket.Count + subheader_ticket.Count + items_ticket.Count + total_ticket.Count + footer_ticket.Count + 6);
            // Custom paper 203 hundredths of an inch wide, and the name string is only a label for
            // this size.
            PaperSize ps = new PaperSize("58mm Series Printer", 203, alto_ticket);

            pd.PrintPage += new PrintPageEventHandler(print_document_imprimir_ticket);
            // StandardPrintController sends the pages without showing a printing status dialog.
            pd.PrintController = new StandardPrintController();
            // Zero margins make the drawing coordinates start at the paper edge.
            pd.DefaultPageSettings.Margins.Left = 0;
            pd.DefaultPageSettings.Margins.Right = 0;
            pd.DefaultPageSettings.Margins.Top = 0;
            pd.DefaultPageSettings.Margins.Bottom = 0;
            pd.DefaultPageSettings.PaperSize = ps;

            pd.Print();
        }

        /// <summary>
        /// Draws nothing visible, and the page exists only to send a job to the printer.
        /// </summary>
        private void print_document_no_imprimir_ticket(object sender, PrintPageEventArgs e)
        {
            System.Drawing.Font f_bold = new System.Drawing.Font("Lucida Console", 8, System.Drawing.FontStyle.Bold);
            System.Drawing.Font font = new System.Drawing.Font("Lucida Console", 8, System.Drawing.FontStyle.Regular);

            System.Drawing.SolidBrush s = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            System.Drawing.Graphics g = e.Graphics;


            g.DrawString("", font, s, 10, 2);
        }
        public void no_imprimir()
        {
            PrintDocument pd = new PrintDocument();

            // A height of one hundredth of an inch keeps the blank job to a minimal page length.
            PaperSize ps = new PaperSize("58mm Series Printer", 203, 1);

            pd.PrintPage += new PrintPageEventHandler(print_document_no_imprimir_ticket);
            pd.PrintController = new StandardPrintController();
            pd.DefaultPageSettings.Margins.Left = 0;
            pd.DefaultPageSettings.Margins.Right = 0;
            pd.DefaultPageSettings.Margins.Top = 0;
            pd.DefaultPageSettings.Margins.Bottom = 0;
            pd.DefaultPageSettings.PaperSize = ps;

            pd.Print();
        }
        /// <summary>
        /// Text drawn as the second line of the cash-in-drawer slip, which must be set before
        /// calling imprimir_corte.
        /// </summary>
        public string corte;

        private void print_document_imprimir_corte(object sender, PrintPageEventArgs e)
        {
            System.Drawing.Font f_bold = new System.Drawing.Font("Lucida Console", 8, System.Drawing.FontStyle.Bold);
            System.Drawing.Font font = new System.Drawing.Font("Lucida Console", 8, System.Drawing.FontStyle.Regular);

            System.Drawing.SolidBrush s = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            System.Drawing.Graphics g = e.Graphics;


            // The three lines land at 15, 25 and 35, inside the fixed 40-unit page height set by
            // imprimir_corte.
            int y = 5;

            g.DrawString("Dinero en caja", font, s, 10, y += 10);
            g.DrawString(corte, font, s, 10, y += 10);
            g.DrawString("¡Hasta la proxima!", font, s, 10, y += 10);
        }
        public void imprimir_corte()
        {
            PrintDocument pd = new PrintDocument();

            // The height is fixed at 40 to hold the three slip lines, whatever the length of
            // corte.
            PaperSize ps = new PaperSize("58mm Series Printer", 203, 40);

            pd.PrintPage += new PrintPageEventHandler(print_document_imprimir_corte);
            pd.PrintController = new StandardPrintController();
            pd.DefaultPageSettings.Margins.Left = 0;
            pd.DefaultPageSettings.Margins.Right = 0;
            pd.DefaultPageSettings.Margins.Top = 0;
            pd.DefaultPageSettings.Margins.Bottom = 0;
            pd.DefaultPageSettings.PaperSize = ps;

            pd.Print();
        }
    }
}
