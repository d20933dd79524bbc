/*
 * Plain property bag for one message; every field except id is a string, so fecha gets no parsing
 * or date checks here.
 */
namespace Punto_de_Venta.Clases.Models
{
    class Messages
    {
        public int id { get; set; }
        public string titulo { get; set; }
        public string cont1 { get; set; }
        public string cont2 { get; set; }
        public string cont3 { get; set; }
        public string enlace { get; set; }
        public string url_img { get; set; }
        public string fecha { get; set; }
    }
}
