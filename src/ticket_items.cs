/*
 * Data-only classes for the parts of a ticket: items, header, subheader, totals and footer.
 * Amounts are held as strings.
 */
namespace Punto_de_Venta
{
    public class ticket_items
    {
        public bool VentaCaja { get; set; }
        public string Cantidad { get; set; }
        public string Nombre { get; set; }
        public string Total { get; set; }
    }

    public class ticket_header
    {
        public string txt_1 { get; set; }
    }

    public class ticket_subheader
    {
        public string txt_1 { get; set; }
    }

    public class ticket_total
    {
        public string texto { get; set; }
        public string cantidad { get; set; }
    }

    public class ticket_footer
    {
        public string text { get; set; }
    }

}
